/*
 * Drives one acquisition job as a workflow run. It passes pause, resume and stop requests to an
 * acquisition controller, and it turns the controller's per-injection events into status changes
 * on the loaded experiment. Each injection status change follows fixed transition rules, is saved
 * through the experiment access and is reported to the run monitor. Every change to the run's own
 * status raises a run-status event. Start must run before injection updates, because they look
 * injections up in the experiment it loads. Registered observable sources are wired to handlers
 * through a nested observer class, and all subscriptions are released after a delay once the
 * controller is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Contracts.DataAccess;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using Brimerel.Xcalibur.Service.Utilities;

namespace Brimerel.Xcalibur.Service.Module.Workflow
{
  internal class StdWorkflowRunController2 : DisposableObject, IWorkflowRunController,
    ILinearWorkflowControllerData
  {
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes calls into the acquisition controller across pause, resume, stop, state checks
    /// and file-name lookups. C# monitor locks are reentrant, so Pause can call Resume while it
    /// already holds this lock.
    /// </summary>
    protected readonly object AcquisitionAccessLock = new object();

    protected readonly IAcquisitionController AcquisitionController;

    private readonly IExperimentAccess _experimentAccess;
    private readonly IExperimentRunMonitor _runMonitor;
    private readonly IEventNotifier _notifier;
    private WorkflowRunStatus _status;
    private IDisposable _streamSubscription;
    /// <summary>
    /// Holds one disposable per registry key. A key with several handlers stores all their
    /// subscriptions combined in a single composite.
    /// </summary>
    private IDictionary<string, IDisposable> _eventSourcesSubscriptions;

    public StdWorkflowRunController2(string jobId, IExperimentAccess experimentAccess,
      IExperimentRunMonitor runMonitor, IAcquisitionController acquisitionController, IEventNotifier notifier,
      ILogger logger, IObservableHandlerRegistry eventHandlerRegistry)
    {
      JobId = jobId;
      _experimentAccess = experimentAccess;
      _logger = logger;
      AcquisitionController = acquisitionController;
      _eventSourcesSubscriptions = new Dictionary<string, IDisposable>();
      // This subscription stays active until the delayed cleanup in Dispose releases it.
      _streamSubscription = AcquisitionController.EventStream.Subscribe(OnAcquisitionEvent);
      _runMonitor = runMonitor;
      _notifier = notifier;
      _notifier.CancelRequested += NotifierOnCancelRequested;
      // Assigning through the property raises an Idle run-status event to the monitor during
      // construction.
      Status = WorkflowRunStatus.Idle;
      NeedUpdateFileName = false;

      foreach (var item in eventHandlerRegistry.Registry)
      {
        foreach (var func in item.Value.Item2)
        {
          var eventProcessor = new EventProcessor(this, func, _logger);
          var disposable = item.Value.Item1.Subscribe(eventProcessor);
          // For example, a key with handlers A and B first stores A's subscription, then replaces
          // it with a composite of A and B, so one Dispose releases both.
          _eventSourcesSubscriptions[item.Key] = _eventSourcesSubscriptions.TryGetValue(item.Key, out var previous)
            ? new System.Reactive.Disposables.CompositeDisposable(previous, disposable) : disposable;
        }
      }
    }

    /// <summary>
    /// Handles only events whose JobId matches this run. Each recognized event name maps to one
    /// injection status, and args that are not injection events are ignored.
    /// </summary>
    private void OnAcquisitionEvent(AcqEventArgs args)
    {
      Console.WriteLine("My Event = " + args.EventName);
      var injectionEvent = args as AcqInjectionEventArgs;
      if (JobId == args.JobId)
        switch (args.EventName)
        {
          case "SampleAcquire":
            if (injectionEvent is not null)
            {
              // The raw file name is recorded before the status moves to Running.
              UpdateCurrentInjectionFileName(injectionEvent.InjectionId);
              UpdateInjectionStatus(injectionEvent.InjectionId, InjectionStatus.Running);
            }

            break;

          case "SampleAbort":
            if (injectionEvent is not null) UpdateInjectionStatus(injectionEvent.InjectionId, InjectionStatus.Aborted);
            break;

          case "SampleError":
            if (injectionEvent is not null) UpdateInjectionStatus(injectionEvent.InjectionId, InjectionStatus.Error);
            break;

          case "SampleDeleted":
            if (injectionEvent is not null) UpdateInjectionStatus(injectionEvent.InjectionId, InjectionStatus.Cutout);
            break;

          case "SampleComplete":
            if (injectionEvent is not null) UpdateInjectionStatus(injectionEvent.InjectionId, InjectionStatus.Complete);
            break;
        }
    }

    /// <summary>
    /// All three capability checks return true, so every status event reports stop, resume and
    /// pause as available.
    /// </summary>
    public bool GetCanPause()
    {
      return true;
    }

    public bool GetCanResume()
    {
      return true;
    }

    public bool GetCanStop()
    {
      return true;
    }

    public string JobId { get; }
    public string WorkflowId { get; private set; }

    public IExperiment Experiment { get; private set; }

    public IInjection CurrentInjection { get; private set; }
    public WorkflowTiming InjectionErrorTiming { get; set; }

    /// <summary>
    /// Every assignment, even of the current value, raises a status event that carries the
    /// capability flags.
    /// </summary>
    public WorkflowRunStatus Status
    {
      get => _status;
      set
      {
        _status = value;
        _runMonitor.RaiseEvent(
          new ExperimentRunStatusEventArgs(JobId, _status, GetCanStop(), GetCanResume(), GetCanPause()));
      }
    }

    public bool IsStartingUp { get; set; }
    public bool IsShuttingDown { get; set; }
    public bool InjectionStopRequested { get; set; }
    public bool IsOverlapError { get; set; }
    public bool? IsAcquiringDuringOverlapError { get; set; }
    public bool WorkflowTerminationRequested { get; set; }
    public bool NeedUpdateFileName { get; }

    [ExcludeFromCodeCoverage]
    public void SetNeedUpdateFileName()
    {
    }

    /// <summary>
    /// Only experiment contexts load the experiment and start acquisition. Other contexts just get
    /// the workflow id and the Started status.
    /// </summary>
    public void Start(WorkflowWorkItemBase workItem, WorkflowContextBase context)
    {
      WorkflowId = JobId;
      if (context is ExperimentWorkflowContextBase data)
      {
        data.JobId = JobId;
        Experiment = _experimentAccess.GetExperiment(data.JobId);
        _runMonitor.RaiseEvent(new ExperimentStartEventArgs(JobId));
        lock (AcquisitionAccessLock)
        {
          // The resume is scheduled 2000 ms later and is not awaited, so Start returns and reports
          // Started before acquisition resumes.
          Task.Delay(2000).ContinueWith(_ => AcquisitionController.Resume(false));
        }
      }

      workItem.WorkflowId = WorkflowId;
      Status = WorkflowRunStatus.Started;
    }

    public void Stop()
    {
      lock (AcquisitionAccessLock)
      {
        // The monitor sees Stopping, then Stopped, around the controller's StopRun. Stop-injection
        // handlers are notified last, with empty args.
        Status = WorkflowRunStatus.Stopping;
        AcquisitionController.StopRun();
        Status = WorkflowRunStatus.Stopped;
        OnStopInjection(EventArgs.Empty);
      }
    }

    public void Resume()
    {
      lock (AcquisitionAccessLock)
      {
        // Acts only when the controller reports paused; otherwise nothing changes and no event
        // fires.
        if (AcquisitionController.IsPaused())
        {
          AcquisitionController.Resume(false);
          Status = WorkflowRunStatus.Started;
          OnResumeInjection(EventArgs.Empty);
        }
      }
    }

    public void Pause()
    {
      lock (AcquisitionAccessLock)
      {
        // Pause toggles: calling it while already paused resumes the run instead.
        if (!AcquisitionController.IsPaused())
        {
          AcquisitionController.Pause();
          Status = WorkflowRunStatus.Paused;
          OnPauseInjection(EventArgs.Empty);
        }
        else
        {
          Resume();
        }
      }
    }

    public void Complete()
    {
    }

    /// <summary>
    /// For an id that is not in the experiment, the index is -1 and the name and group are empty
    /// strings. Stop-injection handlers receive the error args before the monitor does.
    /// </summary>
    public void Error(Guid injectionId, WorkflowTiming source, string message, string detailMessage = null)
    {
      var currentInjection = GetInjectionIndexById(injectionId);
      Status = WorkflowRunStatus.Error;
      var (injectionName, groupId) = GetInjectionNameAndGroupIdById(injectionId);
      var experimentErrorEventArgs = new InjectionErrorEventArgs(JobId, Experiment.ExperimentName, injectionName,
        groupId, injectionId, currentInjection, source, message, detailMessage);
      OnStopInjection(experimentErrorEventArgs);
      _runMonitor.RaiseEvent(experimentErrorEventArgs);
    }

    public void ErrorPostProcessing(Guid injectionId, WorkflowTiming source, string message,
      string detailMessage = null)
    {
    }

    [ExcludeFromCodeCoverage]
    public int Terminate(InjectionStatus voidStatus = InjectionStatus.Stopped)
    {
      voidStatus = InjectionStatus.Stopped;
      WorkflowTerminationRequested = true;

      return Experiment.Injections.Count;
    }

    public bool CheckIsInjectionInActiveState()
    {
      lock (AcquisitionAccessLock)
      {
        return AcquisitionController.CheckIsInjectionInActiveState();
      }
    }

    private void UpdateInjectionStatus(Guid injectionId, InjectionStatus status)
    {
      // Ids that are not found in the experiment are ignored.
      var injection = Experiment.Injections.FirstOrDefault(i => i.Id == injectionId);
      if (injection is not null)
      {
        UpdateInjectionStatus(injection, status);
      }
    }

    private void UpdateInjectionStatus(Injection injection, InjectionStatus status)
    {
      // Requesting the status the injection already has is a no-op.
      if (injection.Status == status) return;
      var currentInjection = Experiment.Injections.IndexOf(injection);
      // The helper may refuse the change, so the status saved and reported afterwards is the
      // injection's actual status, not the requested one.
      UpdateInjectionStatusHelper(currentInjection, injection, status);
      _experimentAccess.UpdateInjectionStatus(injection.Id, injection.Status);
      var supportRuntimeData = injection as ISupportRuntimeData;
      _runMonitor.UpdateInjectionStatus(JobId, injection.Id, currentInjection, injection.Status,
        supportRuntimeData?.RuntimeData);
      // Current-injection tracking follows the requested status, so a Complete that the helper
      // refused still clears CurrentInjection.
      UpdateCurrentInjection(injection, status);

      // Start and end events depend on the applied status: Starting raises a start event, and
      // Complete or Aborted raises an end event with the runtime data.
      if (injection.Status == InjectionStatus.Starting)
        _runMonitor.RaiseEvent(new InjectionStartEventArgs(JobId, injection.Id, currentInjection));

      if (injection.Status == InjectionStatus.Complete || injection.Status == InjectionStatus.Aborted)
        _runMonitor.RaiseEvent(new InjectionEndEventArgs(JobId, injection.Id, currentInjection,
          supportRuntimeData?.RuntimeData));
    }

    private void UpdateCurrentInjection(Injection injection, InjectionStatus status)
    {
      // Running or Skipped makes this the current injection; Stopped, Complete, Error or Aborted
      // clears it; any other status leaves it unchanged.
      if (status == InjectionStatus.Running || status == InjectionStatus.Skipped) CurrentInjection = injection;

      if (status == InjectionStatus.Stopped || status == InjectionStatus.Complete || status == InjectionStatus.Error ||
          status == InjectionStatus.Aborted)
        CurrentInjection = null;
    }

    public void UpdateInjectionStatus(Guid injectionId, InjectionStatus status, bool forcedUpdate)
    {
      var currentInjection = GetInjectionIndexById(injectionId);
      // Unknown ids give -1 and are skipped.
      if (currentInjection > -1)
        UpdateInjectionStatus(currentInjection, status, forcedUpdate);
    }

    public void UpdateInjectionStatus(int currentInjection, InjectionStatus status, bool forcedUpdate = false)
    {
      // The index must be in range for the experiment's injection list.
      var injection = Experiment.Injections[currentInjection];
      UpdateInjectionStatus(injection, status);
    }

    protected virtual void UpdateInjectionStatusHelper(int currentInjection, Injection injection,
      InjectionStatus status)
    {
      // Terminal statuses are final, except that Error may still overwrite them. For example,
      // Complete then Error yields Error, while Error then Complete stays Error.
      if (status != InjectionStatus.Error)
        if (injection.Status == InjectionStatus.Aborted || injection.Status == InjectionStatus.Cutout ||
            injection.Status == InjectionStatus.Error || injection.Status == InjectionStatus.Complete ||
            injection.Status == InjectionStatus.Stopped ||
            injection.Status == InjectionStatus.Skipping) // Once in a status, you can't go back
          return;
      // The previous status is stored even when the change below is not applied.
      if (injection is ISupportRuntimeData supportRuntimeData)
        supportRuntimeData.RuntimeData["injectionPrevStatus"] = injection.Status;
      if (status == InjectionStatus.Complete)
      {
        // Complete is dropped while the run is Stopping, Stopped or in Error, so an injection that
        // finishes during Stop keeps its earlier status, for example Running.
        if (Status != WorkflowRunStatus.Stopped &&
            Status != WorkflowRunStatus.Stopping &&
            Status != WorkflowRunStatus.Error)
        {
          injection.Status = status;
        }
      }
      else
      {
        injection.Status = status;
      }
    }

    private void UpdateCurrentInjectionFileName(Guid injectionId)
    {
      // Empty or whitespace names from the controller leave the injection unchanged.
      lock (AcquisitionAccessLock)
      {
        var fileName = AcquisitionController.GetNameOfInjectionRawFile(injectionId);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
          var currentInjection = GetInjectionIndexById(injectionId);
          UpdateInjectionFileName(currentInjection, fileName);
        }
      }
    }

    public void UpdateInjectionFileName(int currentInjection, string fileName)
    {
      // Sets both name forms in memory, then saves and reports only the full name with its
      // extension.
      var injection = Experiment.Injections[currentInjection];
      injection.RawFileNameWithExtension = fileName;
      injection.RawFileNameWithoutExtension = FileUtilities.GetFullPathWithoutExtension(fileName);
      _experimentAccess.UpdateInjectionFileName(injection.Id, fileName);
      _runMonitor.UpdateInjectionFileName(JobId, injection.Id, currentInjection, fileName);
    }

    public void SkipTo(Guid injectionId)
    {
    }

    public void CompleteStopped()
    {
      // Completing a stopped run repeats the full Stop sequence, including its status events.
      Stop();
    }

    public void StartAcquisition()
    {
    }

    public void DoAcquisitionPrep(ExperimentWorkflowContextBase data)
    {
    }

    private Injection GetInjectionById(Guid injectionId)
    {
      return Experiment.Injections.
        FirstOrDefault(i => i.Id == injectionId);
    }

    private (string name, string groupId) GetInjectionNameAndGroupIdById(Guid injectionId)
    {
      var injection = GetInjectionById(injectionId);
      return injection is not null
        ? (injection.RawFileNameWithoutExtension, injection.GroupId)
        : (string.Empty, string.Empty);
    }

    /// <summary>
    /// Returns -1 when the id is not found, and callers use that value as the not-found marker.
    /// </summary>
    private int GetInjectionIndexById(Guid injectionId)
    {
      var injection = GetInjectionById(injectionId);
      return injection is not null ? Experiment.Injections.IndexOf(injection) : -1;
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);

      // The Disposed status event is raised at once. Ending the experiment, unhooking cancel, the
      // end event and releasing subscriptions happen 2000 ms later on a continuation, so
      // acquisition events can still arrive in between.
      Status = WorkflowRunStatus.Disposed;

      Task.Delay(2000).ContinueWith(_ =>
      {
        AcquisitionController.ExperimentEnded(JobId);
        _notifier.CancelRequested -= NotifierOnCancelRequested;
        _runMonitor.RaiseEvent(new ExperimentEndEventArgs(JobId));
        _streamSubscription.Dispose();
        foreach (var d in _eventSourcesSubscriptions.Values)
        {
          d.Dispose();
        }
      });
    }

    public event EventHandler<EventArgs> PauseInjectionRequested;
    public event EventHandler<EventArgs> ResumeInjectionRequested;
    public event EventHandler<EventArgs> StopInjectionRequested;
    public event EventHandler<EventArgs> StopWorkflowRequested;
    public event EventHandler<string> NotificationFired;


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

    private void NotifierOnCancelRequested(object sender, EventArgs eventArgs)
    {
      // A cancel request from the notifier disposes this controller through the base class.
      base.Dispose();
    }

    /// <summary>
    /// Adapts a registered handler to an observer, so each event from a source is passed to the
    /// handler along with this controller as the workflow data.
    /// </summary>
    private class EventProcessor : IObserver<EventArgs>
    {
      private ILinearWorkflowControllerData _workflowData;
      private Action<EventArgs, IWorkflowControllerData> _handler;
      private ILogger _logger;

      public EventProcessor(ILinearWorkflowControllerData workflowData, Action<EventArgs, IWorkflowControllerData> handler, ILogger logger)
      {
        _workflowData = workflowData;
        _handler = handler;
        _logger = logger;
      }

      [ExcludeFromCodeCoverage]
      public void OnCompleted()
      {
      }

      public void OnError(Exception error)
      {
        // Source errors are only logged; the handler is not called for them.
        _logger.LogError(error, error.Message);
      }

      public void OnNext(EventArgs value)
      {
        _handler(value, _workflowData);
      }
    }
  }
}
