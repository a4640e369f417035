/*
 * Runs one workflow for a job and controls it: it starts a WorkflowCore workflow, tracks the run
 * status, and handles stop, resume, skip, cancel and error requests among the workflow host, the
 * acquisition controller and the run monitor. The current injection index is not kept in a field.
 * It lives in the persisted workflow instance's ExperimentWorkflowContextBase, so every index read
 * or write is a round trip through the host's persistence store. Each assignment to Status is
 * broadcast to the run monitor together with the stop, resume and pause flags. Stop, Resume,
 * StartAcquisition and the cancel handler share a CompareExchange flag, so a call that overlaps
 * another is dropped rather than queued. Start must run first because it sets WorkflowId and, for
 * experiment contexts, Experiment; Dispose unsubscribes, terminates the workflow and removes the
 * folder lock file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Common.Models.Extensions;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Contracts.Configuration;
using Brimerel.Xcalibur.Service.Contracts.DataAccess;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using Brimerel.Xcalibur.Service.Workflow;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    /// <summary>
    /// Disposal runs through the Dispose(bool) override, which drives DefaultDispose and the folder
    /// unlock.
    /// </summary>
    internal class WorkflowRunController : DisposableObject, IWorkflowRunController
    {
        // ReSharper disable once InconsistentNaming
        protected readonly object AcquisitionAccessLock = new object();
        /// <summary>
        /// Name of the hidden file created in the experiment folder while a run holds it; see
        /// LockExperimentFolder.
        /// </summary>
        private const string LockFile = "lock.txt";
        /// <summary>
        /// LockExperimentFolder creates no lock file when the experiment's storage folder matches
        /// this value ordinally.
        /// </summary>
        private const string DefaultFolder = "C:\\";
        private readonly IWorkflowHost _host;
        private readonly IPersistenceProvider _persistenceProvider;
        private readonly IExperimentAccess _experimentAccess;
        private readonly ILogger _logger;
        private readonly ISimpleAuditManager _auditManager;
        private readonly IExperimentRunMonitor _runMonitor;
        private readonly IEventNotifier _notifier;
        private readonly IActionQueueManager _actionQueueManager;
        /// <summary>
        /// Set by LockExperimentFolder and read by UnlockExperimentFolder during Dispose; the
        /// stream stays open for the whole run.
        /// </summary>
        private string _lockFileName;
        private Stream _lockFileStream;
        /// <summary>
        /// 0 means free and 1 means a guarded operation is running. Stop, Resume, StartAcquisition
        /// and the cancel handler take it with CompareExchange, return without acting if it is
        /// already 1, and reset it in finally.
        /// </summary>
        private long _operationLock;
        /// <summary>
        /// Ids of injections re-queued after an overlap error, with each id stored as both key and
        /// value. An entry is removed when its injection receives a new raw file name, and
        /// NeedUpdateFileName stays true while any entry remains.
        /// </summary>
        private Dictionary<Guid, Guid> _reinjections = new Dictionary<Guid, Guid>();
        protected readonly IAcquisitionController AcquisitionController;
        /// <summary>
        /// Position of the last post-processing error, recorded by ErrorPostProcessing. A non-empty
        /// id makes Resume reinject from _errorInjectionIndex through HandleReinjectForOverlap,
        /// which clears the id again.
        /// </summary>
        private Guid _errorInjectionId;
        private int _errorInjectionIndex;
        private WorkflowRunStatus _status;

        public WorkflowRunController(string jobId, IWorkflowHost host, IPersistenceProvider persistenceProvider,
            IExperimentAccess experimentAccess, IExperimentRunMonitor runMonitor,
            IAcquisitionController acquisitionController, IEventNotifier notifier, ILogger logger,
            ISimpleAuditManager auditManager, IActionQueueManager actionQueueManager, GlobalData globalData)
        {
            JobId = jobId;
            _host = host;
            // Unsubscribed in DefaultDispose. HostOnStepError disposes this controller when a
            // workflow reports a step error after it has been terminated.
            _host.OnStepError += HostOnStepError;
            _persistenceProvider = persistenceProvider;
            _experimentAccess = experimentAccess;
            AcquisitionController = acquisitionController;
            _logger = logger;
            _auditManager = auditManager;
            _runMonitor = runMonitor;
            _notifier = notifier;
            GlobalData = globalData;

            // Both notifier handlers are detached again in DefaultDispose so a disposed controller
            // stops reacting.
            _notifier.CancelRequested += NotifierOnCancelRequested;
            _notifier.EventRaised += NotifierOnEventRaised;
            // This assignment goes through the setter, so a Ready status event reaches the monitor
            // during construction. WorkflowId is still null at this point, so GetCanResume sees
            // index -1.
            Status = WorkflowRunStatus.Ready;

            _errorInjectionId = Guid.Empty;
            _actionQueueManager = actionQueueManager;
        }

        public IExperiment Experiment { get; private set; }

        public event EventHandler<EventArgs> PauseInjectionRequested;
        public event EventHandler<EventArgs> ResumeInjectionRequested;
        public event EventHandler<EventArgs> StopInjectionRequested;
        public event EventHandler<EventArgs> StopWorkflowRequested;
        public event EventHandler<string> NotificationFired;

        /// <summary>
        /// Every assignment raises ExperimentRunStatusEventArgs, even when the value is unchanged.
        /// The flags are computed from the new value, and GetCanResume reads the persisted workflow
        /// each time once WorkflowId is set.
        /// </summary>
        public WorkflowRunStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                _runMonitor.RaiseEvent(new ExperimentRunStatusEventArgs(JobId, _status, GetCanStop(), GetCanResume(),
                    GetCanPause()));
            }
        }

        public string JobId { get; }

        public string WorkflowId { get; private set; }

        public bool IsStartingUp { get; set; }

        public bool IsShuttingDown { get; set; }

        public WorkflowTiming InjectionErrorTiming { get; set; }

        public bool InjectionStopRequested { get; set; }

        public bool IsOverlapError { get; set; }

        public bool? IsAcquiringDuringOverlapError { get; set; }

        public bool WorkflowTerminationRequested { get; set; }

        /// <summary>
        /// Raised by SetNeedUpdateFileName and recomputed in UpdateInjectionFileName. When true,
        /// DoAcquisitionPrep asks the acquisition controller for the injection's actual raw file
        /// name.
        /// </summary>
        public bool NeedUpdateFileName { get; private set; }

        /// <summary>
        /// Status of the current injection captured when a running workflow stops or errors. Resume
        /// uses it to decide whether that injection must be queued again.
        /// </summary>
        private InjectionStatus StopErrorTimeInjectionStatus { get; set; }

        private GlobalData GlobalData { get; }

        public void SetNeedUpdateFileName()
        {
            NeedUpdateFileName = true;
        }

        /// <summary>
        /// For experiment contexts, this clears the reinjection state left from an earlier run,
        /// loads the experiment, sets delays and the error action, locks the folder and announces
        /// the start. For every context, it then starts the workflow and records its id on both
        /// this controller and the work item.
        /// </summary>
        public void Start(WorkflowWorkItemBase workItem, WorkflowContextBase context)
        {
            if (context is ExperimentWorkflowContextBase experimentContext)
            {
                _errorInjectionId = Guid.Empty;
                _reinjections.Clear();

                experimentContext.JobId = JobId;

                Experiment = _experimentAccess.GetExperiment(experimentContext.JobId);

                // Each option flag sets one delay on the context to 3000; a flag that is absent
                // leaves that delay as it was.
                if (GlobalData.Options.HasFlag(Options.WaitAfterUserError))
                {
                    experimentContext.PreAcquisitionUserErrorDelay = 3000;
                }

                if (GlobalData.Options.HasFlag(Options.WaitBeforeUserError))
                {
                    experimentContext.PostAcquisitionUserErrorDelay = 3000;
                }

                // Example: with ContinueOnError true, a failed injection leads to RetryInjection;
                // with it false, the run stops.
                experimentContext.ActionOnError = Experiment.Settings.ContinueOnError
                    ? ErrorActionTypes.RetryInjection
                    : ErrorActionTypes.StopRun;

                // The lock file is created before the workflow starts, so it exists for the run's
                // whole lifetime and is removed in Dispose.
                LockExperimentFolder();

                _runMonitor.RaiseEvent(new ExperimentStartEventArgs(JobId));
            }

            // WorkflowId is assigned before Status because the Status setter reaches GetCanResume,
            // which looks up the persisted instance by WorkflowId.
            WorkflowId = StartWorkflow(workItem, context);
            workItem.WorkflowId = WorkflowId;
            Status = WorkflowRunStatus.Started;
        }

        /// <summary>
        /// Blocks until the host returns the new workflow id. The method is virtual so derived
        /// controllers can start the workflow differently.
        /// </summary>
        protected virtual string StartWorkflow(WorkflowWorkItemBase workItem, WorkflowContextBase context)
        {
            return _host.StartWorkflow(workItem.Workflow, workItem.Version, context).Result;
        }

        /// <summary>
        /// Moves the run forward to the given injection. Every injection strictly between the
        /// current one and the target is marked Skipped, and the persisted index is set to one
        /// before the target so the workflow's next step picks the target. Example: with the
        /// current index at 2 and the target at 5, injections 3 and 4 become Skipped and the index
        /// becomes 4. An unknown id, or a target at or before the current index, changes nothing.
        /// </summary>
        public void SkipTo(Guid injectionId)
        {
            var injection = Experiment.Injections.FirstOrDefault(i => i.Id == injectionId);
            if (injection != null)
            {
                var currentInjectionIndex = GetCurrentIndex();
                var nextInjectionIndex = Experiment.Injections.IndexOf(injection);
                if (nextInjectionIndex <= currentInjectionIndex) return;

                lock (AcquisitionAccessLock)
                {
                    for (var i = currentInjectionIndex + 1; i < nextInjectionIndex; i++)
                    {
                        Experiment.Injections[i].Status = InjectionStatus.Skipped;
                    }

                    // SetCurrentIndex is waited on synchronously. A false result, meaning there is
                    // no instance or the context is not an experiment context, ends the skip
                    // before the acquisition queue and the monitor are told; statuses already
                    // marked Skipped stay Skipped.
                    if (!SetCurrentIndex(nextInjectionIndex - 1).Result) return;

                    AcquisitionController.DeleteInjectionsSkipTo(injectionId);

                    // The skipped event carries the target's index, not the index of the last
                    // injection skipped.
                    _runMonitor.RaiseEvent(new ExperimentInjectionSkippedEventArgs(JobId, nextInjectionIndex));
                }
            }
        }

        /// <summary>
        /// Acts only while the status is Started. It captures the current injection's status for a
        /// later Resume, stops acquisition and raises StopInjectionRequested. The final Stopped
        /// status is set later by CompleteStopped.
        /// </summary>
        public virtual void Stop()
        {
            if (Interlocked.CompareExchange(ref _operationLock, 1, 0) == 0)
            {
                try
                {
                    if (Status == WorkflowRunStatus.Started)
                    {
                        var currentIndex = GetCurrentIndex();
                        if (currentIndex > -1)
                        {
                            StopErrorTimeInjectionStatus = Experiment.Injections[currentIndex].Status;
                        }

                        // Stopping is published before StopRun, so the monitor receives CanStop
                        // false before the acquisition call possibly blocks under the lock.
                        Status = WorkflowRunStatus.Stopping;                   
                        lock (AcquisitionAccessLock)
                        {
                            AcquisitionController.StopRun();
                        }

                        OnStopInjection(EventArgs.Empty);
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _operationLock, 0);
                }
            }
        }

        public virtual bool GetCanStop()
        {
            return Status == WorkflowRunStatus.Started;
        }

        /// <summary>
        /// Choice of path. With a known index and a Stopped or Error status, the interrupted
        /// injection may be queued again. With a known index and a Started status, acquisition is
        /// resumed only if the first injection has not run yet. With no index during startup or
        /// shutdown, only the status changes. In every case ResumeInjectionRequested fires at the
        /// end.
        /// </summary>
        public virtual void Resume()
        {
            if (Interlocked.CompareExchange(ref _operationLock, 1, 0) == 0)
            {
                try
                {
                    var currentIndex = GetCurrentIndex();
                    if (currentIndex > -1)
                    {
                        // This interim event reports CanStop true with resume and pause both
                        // false, so resuming is disabled while this call runs; Status itself is
                        // not changed here.
                        _runMonitor.RaiseEvent(new ExperimentRunStatusEventArgs(JobId, Status, true, false, false));

                        var currentInjectionId = Experiment.Injections[currentIndex].Id;
                        if (Status == WorkflowRunStatus.Stopped || Status == WorkflowRunStatus.Error)
                        {
                            // The injection was acquiring, errored or stopped when the run halted,
                            // so it must be acquired again. After an overlap error (error id set),
                            // the whole range from the error index is rebuilt; otherwise only the
                            // current injection is reinserted.
                            if (StopErrorTimeInjectionStatus == InjectionStatus.AcquisitionStarted ||
                                StopErrorTimeInjectionStatus == InjectionStatus.Error  ||
                                StopErrorTimeInjectionStatus == InjectionStatus.Stopped
                            )
                            {
                                Console.Write("Before reinject");

                                string error;
                                if (_errorInjectionId != Guid.Empty)
                                {
                                    HandleReinjectForOverlap(currentIndex, currentInjectionId, out error);
                                }
                                else
                                {
                                    lock (AcquisitionAccessLock)
                                    {
                                        AcquisitionController.InsertInjection(JobId, Experiment, currentInjectionId, out error);
                                    }
                                }

                                // An empty error string from the reinsert means success, and the
                                // run returns to Started.
                                if (string.IsNullOrEmpty(error))
                                {
                                    NotificationFired?.Invoke(this, "WorkflowResumed");
                                    Status = WorkflowRunStatus.Started;
                                }
                                else
                                {
                                    // On failure, acquisition is stopped unless it is paused, and
                                    // the run enters Error with NextInjection timing, which
                                    // captures no new snapshot because Status is no longer
                                    // Started.
                                    _logger.LogError($"Unable to resume : {error}");
                                    lock (AcquisitionAccessLock)
                                    {
                                        if (!AcquisitionController.IsPaused()) AcquisitionController.StopRun();
                                    }

                                    Error(currentInjectionId, WorkflowTiming.NextInjection, "Unable to resume", error);
                                }
                            }
                            else
                            {
                                // Any other captured status, for example Pending, needs no
                                // reinsert, so the run simply returns to Started.
                                NotificationFired?.Invoke(this, "WorkflowResumed");
                                Status = WorkflowRunStatus.Started;
                            }
                        }
                        else if (Status == WorkflowRunStatus.Started)
                        {
                            // The run is already Started, but the first injection is still Pending
                            // or Error, so acquisition is resumed. Only AcqXExperiment runs get
                            // this Resume(false) call.
                            if (currentIndex == 0 && (Experiment.Injections[0].Status == InjectionStatus.Pending ||
                                                      Experiment.Injections[0].Status == InjectionStatus.Error))
                            {
                                lock (AcquisitionAccessLock)
                                {
                                    if (Experiment is AcqXExperiment)
                                    {
                                        AcquisitionController.Resume(false);
                                    }
                                }
                            }
                        }
                    }
                    else if (IsStartingUp || IsShuttingDown)
                    {
                        NotificationFired?.Invoke(this, "WorkflowResumed");
                        Status = WorkflowRunStatus.Started;
                    }
                    else
                    {
                        _logger.LogError("Unable to resume");
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _operationLock, 0);
                }
            }

            // This event is raised outside the guard, so it fires even when another operation held
            // _operationLock and this call did nothing else.
            ResumeInjectionRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pause changes no status and has no effect unless something subscribes to
        /// PauseInjectionRequested.
        /// </summary>
        public virtual void Pause()
        {
            PauseInjectionRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The base controller always reports pause as unavailable; derived classes may override
        /// this.
        /// </summary>
        public virtual bool GetCanPause()
        {
            return false;
        }

        /// <summary>
        /// Follows the Resume branches that can change status. It returns true for a known index
        /// with Stopped or Error, or for no index during startup or shutdown. It returns false for
        /// Started even though Resume still acts in that case.
        /// </summary>
        public virtual bool GetCanResume()
        {
            var currentIndex = GetCurrentIndex();
            if (currentIndex > -1)
            {
                if (Status == WorkflowRunStatus.Stopped || Status == WorkflowRunStatus.Error)
                {
                    return true;
                }
            }
            else if (IsStartingUp || IsShuttingDown)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Marks the persisted context as terminated once. A context already terminated, or an
        /// instance that is missing, causes no write.
        /// </summary>
        public void Complete()
        {
            var workflowInstance = _persistenceProvider.GetWorkflowInstance(WorkflowId).Result;
            if (workflowInstance != null)
            {
                var data = workflowInstance.Data as WorkflowContextBase;
                if (data != null && !data.IsTerminated)
                {
                    data.IsTerminated = true;
                    _persistenceProvider.PersistWorkflow(workflowInstance);
                }
            }
        }

        /// <summary>
        /// Records an error found after acquisition without halting the run: Status is not changed
        /// and no stop is requested. It stores the error position for the next Resume, resets the
        /// pending reinjections, logs, audits and raises the error event, then marks the injection
        /// PostProcessingFailed.
        /// </summary>
        public void ErrorPostProcessing(Guid injectionId, WorkflowTiming source, string message, string detailMessage = null)
        {
            var index = GetInjectionIndexById(injectionId);
            _errorInjectionId = injectionId;
            _errorInjectionIndex = index;

            // A new overlap error starts a new reinjection set, so ids left from an earlier
            // reinjection are dropped.
            _reinjections.Clear();

            var currentIndex = GetCurrentIndex();
            if (Status == WorkflowRunStatus.Started)
            {
                if (currentIndex > -1)
                {
                    StopErrorTimeInjectionStatus = Experiment.Injections[currentIndex].Status;
                }
            }

            var (name, group) = GetInjectionNameAndGroupIdById(injectionId);
            var eventArgs = new InjectionErrorEventArgs(JobId, Experiment.ExperimentName, name, group, injectionId,
                index, source, message, detailMessage);

            _logger.LogError($"[ErrorPostProcessing] {eventArgs}{Environment.NewLine}{eventArgs.Message}{Environment.NewLine}{eventArgs.DetailMessage}");

            _auditManager.LogEventRecord("XcalService.Workflow", eventArgs.ToString(), eventArgs.Message);

            // Sets the tri-state acquiring flag back to unknown and marks this error as an overlap
            // error.
            IsAcquiringDuringOverlapError = null;
            IsOverlapError = true;

            _runMonitor.RaiseEvent(eventArgs);

            // Don't call Error, only update the injection status to failed
            Injection.SetErrorDetails(Experiment.Injections[index], "Post Processing Issue");
            UpdateInjectionStatus(index, InjectionStatus.PostProcessingFailed);
        }

        /// <summary>
        /// Puts the run into Error. The injection status is captured only when the run was Started,
        /// so a second error while already in Error keeps the first snapshot.
        /// StopInjectionRequested receives the InjectionErrorEventArgs and is raised before the
        /// monitor event.
        /// </summary>
        public void Error(Guid injectionId, WorkflowTiming source, string message, string detailMessage = null)
        {
            var index = GetInjectionIndexById(injectionId);

            if (Status == WorkflowRunStatus.Started)
            {
                if (index > -1)
                {
                    StopErrorTimeInjectionStatus = Experiment.Injections[index].Status;
                }
            }

            Status = WorkflowRunStatus.Error;

            var (name, group) = GetInjectionNameAndGroupIdById(injectionId);
            var eventArgs = new InjectionErrorEventArgs(JobId, Experiment.ExperimentName, name, group, injectionId,
                index, source, message, detailMessage);

            _logger.LogError($"[WorkflowRunController.Error]{eventArgs}{Environment.NewLine}{eventArgs.Message}{Environment.NewLine}{eventArgs.DetailMessage}");

            _auditManager.LogEventRecord("XcalService.Workflow", eventArgs.ToString(), eventArgs.Message);

            OnStopInjection(eventArgs);
            _runMonitor.RaiseEvent(eventArgs);
        }

        /// <summary>
        /// An id that matches no injection is ignored silently.
        /// </summary>
        public void UpdateInjectionStatus(Guid injectionId, InjectionStatus status, bool forcedUpdate)
        {
            var index = GetInjectionIndexById(injectionId);
            if (index > -1)
            {
                UpdateInjectionStatus(index, status, forcedUpdate);
            }
        }

        /// <summary>
        /// Stopped or Completed updates for QC and MatrixBlank injections are ignored unless
        /// forcedUpdate is set; other statuses pass through. The later events follow the
        /// injection's resulting status, not the requested one. Example: Completed requested while
        /// the run is Stopped leaves the old status, so no end event fires and the monitor receives
        /// the old status.
        /// </summary>
        public void UpdateInjectionStatus(int currentInjection, InjectionStatus status, bool forcedUpdate = false)
        {
            var injection = Experiment.Injections[currentInjection];

            if ((injection.Type == "QC" ||
                 injection.Type == "MatrixBlank") &&
                (status == InjectionStatus.Stopped || status == InjectionStatus.Completed) && !forcedUpdate)
            {
                return;
            }

            UpdateInjectionStatusHelper(currentInjection, injection, status, forcedUpdate);

            if (injection.Status == InjectionStatus.Started)
            {
                _runMonitor.RaiseEvent(new InjectionStartEventArgs(JobId, injection.Id, currentInjection));
            }

            var supportRuntimeData = injection as ISupportRuntimeData;
            _runMonitor.UpdateInjectionStatus(JobId, injection.Id, currentInjection, injection.Status,
                supportRuntimeData?.RuntimeData);

            if (injection.Status == InjectionStatus.Completed)
            {
                _runMonitor.RaiseEvent(new InjectionEndEventArgs(JobId, injection.Id, currentInjection,
                    supportRuntimeData?.RuntimeData));
            }
        }

        /// <summary>
        /// An unforced Completed is applied only while the run is neither Stopped nor Error. The
        /// status stored through _experimentAccess is the injection's value after this decision,
        /// whether or not it changed.
        /// </summary>
        protected virtual void UpdateInjectionStatusHelper(int currentInjection, Injection injection, InjectionStatus status, bool forcedUpdate = false)
        {
            if (!forcedUpdate && status == InjectionStatus.Completed)
            {
                if (Status != WorkflowRunStatus.Stopped && Status != WorkflowRunStatus.Error)
                {
                    injection.Status = status;
                }
            }
            else
            {
                injection.Status = status;
            }

            _experimentAccess.UpdateInjectionStatus(injection.Id, injection.Status);
        }

        /// <summary>
        /// Stores the full name and the name without extension, persists them and notifies the
        /// monitor, then takes the injection out of the reinjection set. Example: with two
        /// reinjections pending, NeedUpdateFileName stays true after the first rename and becomes
        /// false after the second. An empty set also clears a flag raised by SetNeedUpdateFileName.
        /// </summary>
        public void UpdateInjectionFileName(int currentInjection, string fileName)
        {
            var injection = Experiment.Injections[currentInjection];

            injection.RawFileNameWithExtension = fileName;
            injection.RawFileNameWithoutExtension = GetFullPathWithoutExtension(fileName);

            _experimentAccess.UpdateInjectionFileName(injection.Id, fileName);

            _runMonitor.UpdateInjectionFileName(JobId, injection.Id, currentInjection, fileName);

            if (_reinjections.ContainsKey(injection.Id))
            {
                _reinjections.Remove(injection.Id);
            }

            NeedUpdateFileName = _reinjections.Count != 0;
        }

        /// <summary>
        /// Example: "data\\run1.raw" becomes "data\\run1". A null path gives an empty string, and a
        /// path whose directory name is null, such as a root path, throws
        /// InvalidOperationException.
        /// </summary>
        private static string GetFullPathWithoutExtension(string path)
        {
            if (path == null) return string.Empty;
            return Path.Combine(Path.GetDirectoryName(path) ?? throw new InvalidOperationException(),
                Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>
        /// Completes a stop begun by Stop. Stopped is published before acquisition is told to stop
        /// again under the lock.
        /// </summary>
        public void CompleteStopped()
        {
            Status = WorkflowRunStatus.Stopped;
            lock (AcquisitionAccessLock)
            {
                AcquisitionController.StopRun();
            }
        }

        /// <summary>
        /// Resumes acquisition unless an injection stop has been requested. The call is dropped if
        /// another guarded operation is running.
        /// </summary>
        public void StartAcquisition()
        {
            if (Interlocked.CompareExchange(ref _operationLock, 1, 0) == 0)
            {
                try
                {
                    if (!InjectionStopRequested)
                    {
                        lock (AcquisitionAccessLock)
                        {
                            AcquisitionController.Resume(false);
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _operationLock, 0);
                }
            }
        }

        /// <summary>
        /// Pausing acquisition, marking the injection AcquisitionStarted and correcting its file
        /// name all happen under one lock, so the acquisition controller cannot change in between.
        /// The raw file name is fetched when reinjections are pending or the name repeats an
        /// earlier injection's name; a blank reply keeps the old name.
        /// </summary>
        public void DoAcquisitionPrep(ExperimentWorkflowContextBase data)
        {
            lock (AcquisitionAccessLock)
            {
                if (Experiment is AcqXExperiment)
                {
                    AcquisitionController.Pause();
                }

                UpdateInjectionStatus(data.CurrentInjection, InjectionStatus.AcquisitionStarted);

                if (NeedUpdateFileName || RawFileNameUsedInPreviousInjection(data.CurrentInjection))
                {
                    var nameOfInjectionRawFile =
                        AcquisitionController.GetNameOfInjectionRawFile(Experiment.Injections[data.CurrentInjection].Id);
                    if (!string.IsNullOrWhiteSpace(nameOfInjectionRawFile))
                    {
                        UpdateInjectionFileName(data.CurrentInjection, nameOfInjectionRawFile);
                    }
                }
            }
        }

        /// <summary>
        /// This query runs without AcquisitionAccessLock.
        /// </summary>
        public bool CheckIsInjectionInActiveState()
        {
            return AcquisitionController.CheckIsInjectionInActiveState();
        }

        /// <summary>
        /// Flags termination, voids every non-terminal injection after the current one (the current
        /// one is kept) and clears the acquisition controller's pending queue. It returns the first
        /// index voided, or -1 when the persisted instance cannot be read.
        /// </summary>
        public int Terminate(InjectionStatus voidStatus = InjectionStatus.Canceled)
        {
            int index;
            lock (AcquisitionAccessLock)
            {
                WorkflowTerminationRequested = true;

                index = VoidRestOfInjections(false, voidStatus);
                AcquisitionController.DeleteAllPendingInjections();
            }

            return index;
        }

        /// <summary>
        /// The unlock runs in finally, so the lock file is released even if base disposal or
        /// DefaultDispose throws. DefaultDispose always receives true, whatever disposing is.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
                DefaultDispose(true);
            }
            finally
            {
                UnlockExperimentFolder();
            }
        }

        /// <summary>
        /// The order is: publish Disposing, detach handlers, ask the host to terminate the
        /// workflow, then, after a 2000 ms delay on a continuation nobody awaits, tell acquisition
        /// the experiment ended and raise the end event. Dispose returns before that continuation
        /// runs, and the continuation runs outside AcquisitionAccessLock. With resume true, paused
        /// acquisition is resumed there with true.
        /// </summary>
        protected virtual void DefaultDispose(bool resume)
        {
            Status = WorkflowRunStatus.Disposing;
            _host.OnStepError -= HostOnStepError;
            _notifier.CancelRequested -= NotifierOnCancelRequested;
            _notifier.EventRaised -= NotifierOnEventRaised;

            // Ask Host to stop
            if (!string.IsNullOrWhiteSpace(WorkflowId))
            {
                _host.TerminateWorkflow(WorkflowId);
            }

            Task.Delay(2000).ContinueWith(_ =>
            {
                AcquisitionController.ExperimentEnded(JobId);

                _runMonitor.RaiseEvent(new ExperimentEndEventArgs(JobId));

                if (resume && AcquisitionController.IsPaused())
                    AcquisitionController.Resume(true);
            });
        }

        /// <summary>
        /// Every step error is logged. Disposal follows only when the reporting workflow's status
        /// is already Terminated.
        /// </summary>
        protected virtual void HostOnStepError(WorkflowInstance workflow, WorkflowStep step, Exception exception)
        {
            _logger.LogError(exception,
                $"WorkflowId = {workflow.Id}, Status = {workflow.Status}, Step = {step.Name}, Exception = {exception.Message}");
            if (workflow.Status == WorkflowStatus.Terminated)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Walks backward from the current index to the error index. For each injection it keeps
        /// its original raw file name, adds it to the reinjection set, resets it to Pending and
        /// clears its error details. It then inserts the list at the reference injection and
        /// rewinds the persisted index to the error index. Example: an error at 3 with the current
        /// index at 5 resets 5, 4 and 3, in that order.
        /// </summary>
        private void HandleReinjectForOverlap(int currentIndex, Guid currentInjectionId, out string error)
        {
            // The action queue is resumed before AcquisitionAccessLock is taken.
            _actionQueueManager.ResumeExperiment();

            lock (AcquisitionAccessLock)
            {
                var rebuildOriginalFileNames = new List<(Guid, string)>();
                for (var index = currentIndex; index >= _errorInjectionIndex; index--)
                {
                    var supportRT = Experiment.Injections[index] as ISupportRuntimeData;
                    var originalRawFileName = Experiment.Injections[index].RawFileNameWithoutExtension;
                    if (supportRT != null)
                    {
                        // The original name is stored in RuntimeData only the first time, so
                        // repeated reinjections keep reusing the first name rather than a renamed
                        // one.
                        if (supportRT.RuntimeData.ContainsKey("originalRawFileName"))
                        {
                            originalRawFileName = (string)supportRT.RuntimeData["originalRawFileName"];
                        }
                        else
                        {
                            supportRT.RuntimeData.Add("originalRawFileName",
                                Experiment.Injections[index].RawFileNameWithoutExtension);
                        }
                    }

                    rebuildOriginalFileNames.Add((Experiment.Injections[index].Id, originalRawFileName));

                    _reinjections.Add(Experiment.Injections[index].Id, Experiment.Injections[index].Id);

                    UpdateInjectionStatus(index, InjectionStatus.Pending);
                    Injection.DeleteErrorDetails(Experiment.Injections[index]);
                }

                AcquisitionController.InsertInjectionAtReferenceInjection(JobId, Experiment,
                    rebuildOriginalFileNames, currentInjectionId, out error);

                _errorInjectionId = Guid.Empty;

                // If the rewind fails, the run enters Error here and the error string is set.
                // Resume then also sees the non-empty error and takes its failure path.
                if (!SetCurrentIndex(_errorInjectionIndex).Result)
                {
                    error = $"Cannot set current index to {_errorInjectionIndex}";
                    Error(currentInjectionId, WorkflowTiming.NextInjection, "Unable to resume", error);
                }
            }
        }

        /// <summary>
        /// Side effect: the first call for an injection with runtime data records its original name
        /// without extension. The method then reports whether any earlier injection has exactly the
        /// same full raw file name, compared as case-sensitive strings. Example: index 4 returns
        /// true if its name equals index 1's name; index 0 always returns false.
        /// </summary>
        private bool RawFileNameUsedInPreviousInjection(int currentInjectionIndex)
        {
            var supportRT = Experiment.Injections[currentInjectionIndex]as ISupportRuntimeData;
            if (supportRT != null && !supportRT.RuntimeData.ContainsKey("originalRawFileName"))
            {
                supportRT.RuntimeData.Add("originalRawFileName",
                    Experiment.Injections[currentInjectionIndex].RawFileNameWithoutExtension);
            }

            if (currentInjectionIndex > 0)
            {
                var currentFileName = Experiment.Injections[currentInjectionIndex].RawFileNameWithExtension;
                for (var index = currentInjectionIndex - 1; index >= 0; index--)
                {
                    if (Experiment.Injections[index].RawFileNameWithExtension == currentFileName)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void NotifierOnCancelRequested(object sender, EventArgs eventArgs)
        {
            // The flag is set before the guard, so termination is recorded even when another
            // operation holds _operationLock and the rest of this handler is skipped.
            WorkflowTerminationRequested = true;
            if (Interlocked.CompareExchange(ref _operationLock, 1, 0) == 0)
            {
                try
                {
                    int index;
                    // In a Stopped or Error run nothing is acquiring, so the current injection is
                    // voided as well and the workflow is asked to stop.
                    if (Status == WorkflowRunStatus.Stopped || Status == WorkflowRunStatus.Error)
                    {
                        index = VoidRestOfInjections(true);
                        StopWorkflowRequested?.Invoke(this, EventArgs.Empty);
                    }
                    else if (GetCurrentIndex() == 0 && (Experiment.Injections[0].Status == InjectionStatus.Pending ||
                                                        Experiment.Injections[0].Status == InjectionStatus.Error))
                    {
                        // Fire and forget and stop the run
                        Task.Run(() =>
                        {
                            lock (AcquisitionAccessLock)
                            {
                                AcquisitionController.StopRun();
                            }
                        });
                        index = VoidRestOfInjections(true);

                        StopWorkflowRequested?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        // In every other case the current injection is left to finish, and only
                        // the injections after it are voided.
                        index = VoidRestOfInjections(false);
                    }

                    // The abort event carries the first voided index, or -1 if the persisted
                    // instance was not found.
                    _runMonitor.RaiseEvent(new ExperimentAbortedEventArgs(JobId, index));
                }
                finally
                {
                    Interlocked.Exchange(ref _operationLock, 0);
                }
            }
        }

        /// <summary>
        /// Passes the notifier's notification strings on to NotificationFired subscribers.
        /// </summary>
        private void NotifierOnEventRaised(object sender, string e)
        {
            NotificationFired?.Invoke(this, e);
        }

        /// <summary>
        /// Voids injections from the current one or the next one up to the context's
        /// InjectionCount. Example: with includeCurrent false, current 2 and count 6, injections 3
        /// to 5 are changed. New statuses go to the in-memory injections and the run monitor, and
        /// terminal statuses are left as they are. The return value is the start index, or -1 when
        /// the instance or context is missing.
        /// </summary>
        private int VoidRestOfInjections(bool includeCurrent, InjectionStatus voidStatus = InjectionStatus.Canceled)
        {
            var workflowInstance = _host.PersistenceStore.GetWorkflowInstance(WorkflowId).Result;
            if (workflowInstance != null)
            {
                if (workflowInstance.Data is ExperimentWorkflowContextBase data)
                {
                    var index = includeCurrent ? data.CurrentInjection : data.CurrentInjection + 1;
                    if (index == -1) index = 0; // 0 if current index is -1

                    for (var i = index; i < data.InjectionCount; i++)
                    {
                        var injection = Experiment.Injections[i];
                        var supportRT = injection as ISupportRuntimeData;
                        if (!IsTerminalStatus(injection.Status))
                        {
                            Experiment.Injections[i].Status = voidStatus;
                            _runMonitor.UpdateInjectionStatus(JobId, injection.Id, i, injection.Status,
                                supportRT?.RuntimeData);
                        }
                    }

                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Error, Stopped and PostProcessingFailed are not in this list, so VoidRestOfInjections
        /// overwrites them.
        /// </summary>
        private bool IsTerminalStatus(InjectionStatus status)
        {
            return status == InjectionStatus.Completed ||
                   status == InjectionStatus.Canceled ||
                   status == InjectionStatus.Failed ||
                   status == InjectionStatus.Skipped;
        }

        /// <summary>
        /// Example: an InjectionCount of 5 with the current index at 4 returns true. Without a
        /// workflow id or an experiment context it returns false.
        /// </summary>
        protected bool IsRunningLastInjection()
        {
            if (string.IsNullOrWhiteSpace(WorkflowId))
                return false;

            var workflowInstance = _host.PersistenceStore.GetWorkflowInstance(WorkflowId).Result;
            if (workflowInstance != null)
            {
                if (workflowInstance.Data is ExperimentWorkflowContextBase data)
                {
                    return data.InjectionCount == data.CurrentInjection + 1;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns -1 when there is no workflow id, no persisted instance or no experiment context.
        /// Each call reads the store again, so the value always reflects the persisted index.
        /// </summary>
        protected int GetCurrentIndex()
        {
            if (string.IsNullOrWhiteSpace(WorkflowId))
                return -1;

            var workflowInstance = _host.PersistenceStore.GetWorkflowInstance(WorkflowId).Result;
            if (workflowInstance != null)
            {
                if (workflowInstance.Data is ExperimentWorkflowContextBase data)
                {
                    return data.CurrentInjection;
                }
            }

            return -1;
        }

        /// <summary>
        /// Writes the index into the persisted context and waits for it to be saved. It returns
        /// false when there is no instance or no experiment context, so nothing is written.
        /// </summary>
        private async Task<bool> SetCurrentIndex(int index)
        {
            var workflowInstance = _host.PersistenceStore.GetWorkflowInstance(WorkflowId).Result;
            if (workflowInstance != null)
            {
                if (workflowInstance.Data is ExperimentWorkflowContextBase data)
                {
                    data.CurrentInjection = index;

                    await _host.PersistenceStore.PersistWorkflow(workflowInstance);
                    return true;
                }
            }

            return false;
        }

        private Injection GetInjectionById(Guid injectionId)
        {
            return Experiment.Injections.FirstOrDefault(i => i.Id == injectionId);
        }

        /// <summary>
        /// Returns the injection's position in Experiment.Injections, or -1 when no injection has
        /// the id.
        /// </summary>
        private int GetInjectionIndexById(Guid injectionId)
        {
            var injection = GetInjectionById(injectionId);
            return injection?.Let(inj => Experiment.Injections.IndexOf(inj)) ?? -1;
        }

        /// <summary>
        /// Only AcqXExperiment runs stored outside DefaultFolder get a lock file. The file is
        /// created with CreateNew and kept open for the run, and it is hidden. If it already exists
        /// or cannot be created, the failure is logged and Start carries on.
        /// </summary>
        private void LockExperimentFolder()
        {
            if (!(Experiment is AcqXExperiment)) return;

            var folder = Experiment.StorageFolder;
            if (string.CompareOrdinal(DefaultFolder, folder) == 0) return;

            var experimentFolder = Experiment.ExperimentPath;
            if (Directory.Exists(experimentFolder))
            {
                _lockFileName = Path.Combine(experimentFolder, LockFile);
            }

            try
            {
                _lockFileStream = File.Open(_lockFileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                File.SetAttributes(_lockFileName, FileAttributes.Hidden);
            }
            catch (Exception ex)
            {
                _logger.LogError("Unable to create temp file " + _lockFileName, ex);
            }
        }

        /// <summary>
        /// The stream is closed and the file deleted only when the file exists; any failure there
        /// is logged and not thrown, so Dispose can finish.
        /// </summary>
        private void UnlockExperimentFolder()
        {
            if (!(Experiment is AcqXExperiment)) return;
            
            if (File.Exists(_lockFileName))
            {
                try
                {
                    _lockFileStream.Close();
                    _lockFileStream.Dispose();
                    File.Delete(_lockFileName);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Unable to delete temp file " + _lockFileName, ex);
                }
            }
        }

        /// <summary>
        /// The name returned is the raw file name without extension, followed by the group id; an
        /// unknown id gives two empty strings.
        /// </summary>
        private (string, string) GetInjectionNameAndGroupIdById(Guid injectionId)
        {
            var injection = GetInjectionById(injectionId);
            return injection == null
                ? (string.Empty, string.Empty)
                : (injection.RawFileNameWithoutExtension, injection.GroupId);
        }

        /// <summary>
        /// These protected raisers let derived controllers fire the injection events. Pause and
        /// Resume in this class invoke the events directly instead.
        /// </summary>
        protected void OnPauseInjection(EventArgs e)
        {
            PauseInjectionRequested?.Invoke(this, e);
        }

        protected void OnResumeInjection(EventArgs e)
        {
            ResumeInjectionRequested?.Invoke(this, e);
        }

        protected void OnStopInjection(EventArgs e)
        {
            StopInjectionRequested?.Invoke(this, e);
        }
    }
}
