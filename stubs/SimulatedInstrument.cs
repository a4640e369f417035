// Stand-in for the instrument (IAcquisitionController): a plain simulated instrument. It runs the submitted
// sequences in order, one injection after another with a short fixed wait for each, and reports what happens
// on its event stream. It acquires no data and writes no raw file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;

namespace Brimerel.Xcalibur.Stubs
{
    public class SimulatedInstrument : IAcquisitionController, IDisposable
    {
        private readonly object _lock = new object();
        private readonly ISubject<AcqEventArgs> _events = Subject.Synchronize(new Subject<AcqEventArgs>());
        private readonly LinkedList<Sequence> _sequences = new LinkedList<Sequence>();
        private readonly Dictionary<Guid, string> _rawFileNames = new Dictionary<Guid, string>();
        private readonly Dictionary<Guid, string> _rawFileBaseNames = new Dictionary<Guid, string>();
        private readonly HashSet<string> _usedRawFileNames = new HashSet<string>();
        private readonly ManualResetEventSlim _abort = new ManualResetEventSlim();
        private readonly TimeSpan _injectionStepTime;
        private Sequence _current;
        private Guid? _currentInjectionId;
        private bool _paused;
        private bool _submittingAcquireX;
        private bool _disposed;

        public SimulatedInstrument(TimeSpan injectionStepTime)
        {
            _injectionStepTime = injectionStepTime;
            new Thread(RunSequences) { IsBackground = true, Name = "SimulatedInstrument" }.Start();
        }

        public event Func<string, bool> DeleteExperiment;

        public IObservable<AcqEventArgs> EventStream => _events;

        // An experiment deleted at the instrument: the service is asked to delete it
        public bool DeleteAtInstrument(string jobId)
        {
            return DeleteExperiment?.Invoke(jobId) ?? false;
        }

        public bool Submit(string jobId, IExperiment experiment, out string errorMessage)
        {
            var settings = experiment.Settings;
            if (experiment.Injections.Count == 0 && string.IsNullOrWhiteSpace(settings.StartupInstrumentMethod) &&
                string.IsNullOrWhiteSpace(settings.ShutdownInstrumentMethod))
            {
                errorMessage = $"Sequence {experiment.ExperimentName} has no injections";
                return false;
            }

            var missingMethod = new[] { settings.StartupInstrumentMethod, settings.ShutdownInstrumentMethod }
                .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m) && !File.Exists(m));
            if (missingMethod != null)
            {
                errorMessage = $"Instrument method {missingMethod} not found";
                return false;
            }

            var sequence = new Sequence(jobId, experiment);
            lock (_lock)
            {
                if (settings.Priority)
                {
                    _sequences.AddFirst(sequence);
                }
                else
                {
                    _sequences.AddLast(sequence);
                }

                Monitor.PulseAll(_lock);
            }

            errorMessage = null;
            return true;
        }

        public void RemoveSequence(Guid sequenceId)
        {
            lock (_lock)
            {
                var sequence = _sequences.FirstOrDefault(s => s.JobId == sequenceId.ToString());
                if (sequence != null)
                {
                    _sequences.Remove(sequence);
                }
            }
        }

        public bool DeletePendingExperiment(string jobId)
        {
            Sequence sequence;
            lock (_lock)
            {
                sequence = _sequences.FirstOrDefault(s => s.JobId == jobId);
                if (sequence == null)
                {
                    return false;
                }

                _sequences.Remove(sequence);
            }

            RaiseSamplesDeleted(jobId, sequence.Pending);
            return true;
        }

        public bool DeleteAllPendingInjections()
        {
            Sequence sequence;
            List<Injection> deleted;
            lock (_lock)
            {
                sequence = _current;
                if (sequence == null)
                {
                    return false;
                }

                deleted = sequence.Pending.ToList();
                sequence.Pending.Clear();
                Monitor.PulseAll(_lock);
            }

            RaiseSamplesDeleted(sequence.JobId, deleted);
            return true;
        }

        public void DeleteInjectionsSkipTo(Guid injectionId)
        {
            Sequence sequence;
            List<Injection> deleted;
            lock (_lock)
            {
                sequence = _current;
                if (sequence == null || sequence.Pending.All(i => i.Id != injectionId))
                {
                    return;
                }

                deleted = sequence.Pending.TakeWhile(i => i.Id != injectionId).ToList();
                sequence.Pending.RemoveAll(deleted.Contains);
            }

            RaiseSamplesDeleted(sequence.JobId, deleted);
        }

        public void InsertInjection(string jobId, IExperiment experiment, Guid injectionId, out string error)
        {
            InsertInjections(jobId, experiment, new[] { injectionId }, out error);
        }

        public void InsertInjectionAtReferenceInjection(string jobId, IExperiment experiment,
            List<(Guid, string)> injections, Guid referenceInjectionId, out string error)
        {
            lock (_lock)
            {
                foreach (var (id, originalRawFileName) in injections.Where(i => !string.IsNullOrEmpty(i.Item2)))
                {
                    _rawFileBaseNames[id] = originalRawFileName;
                }
            }

            InsertInjections(jobId, experiment, injections.Select(i => i.Item1), out error);
        }

        // The simulated instrument keeps nothing of an experiment once its sequence has run
        public void ExperimentEnded(string jobId)
        {
        }

        public string GetNameOfInjectionRawFile(Guid injectionId)
        {
            lock (_lock)
            {
                if (_rawFileNames.TryGetValue(injectionId, out var rawFileName))
                {
                    return rawFileName;
                }

                var injection = _sequences.Append(_current).Where(s => s != null)
                    .SelectMany(s => s.Experiment.Injections).FirstOrDefault(i => i.Id == injectionId);
                if (injection == null)
                {
                    return null;
                }

                // A raw file name is never used twice: a re-injection gets a new one
                var baseName = Path.Combine(injection.PathToRawFileDirectory ?? string.Empty,
                    _rawFileBaseNames.TryGetValue(injectionId, out var name) ? name : Path.GetFileNameWithoutExtension(injection.RawFileNameWithExtension));
                rawFileName = baseName + ".raw";
                for (var suffix = 2; !_usedRawFileNames.Add(rawFileName); suffix++)
                {
                    rawFileName = $"{baseName}_{suffix}.raw";
                }

                _rawFileNames[injectionId] = rawFileName;
                return rawFileName;
            }
        }

        public bool CheckIsInjectionInActiveState()
        {
            lock (_lock)
            {
                return _currentInjectionId != null;
            }
        }

        public bool IsPaused()
        {
            lock (_lock)
            {
                return _paused;
            }
        }

        // Takes effect before the next injection
        public bool Pause()
        {
            lock (_lock)
            {
                var wasPaused = _paused;
                _paused = true;
                return !wasPaused;
            }
        }

        public void Resume(bool experimentEnded)
        {
            lock (_lock)
            {
                _paused = false;
                Monitor.PulseAll(_lock);
            }
        }

        // Aborts the injection being acquired and pauses
        public void StopRun()
        {
            lock (_lock)
            {
                _paused = true;
                if (_currentInjectionId != null)
                {
                    _abort.Set();
                }
            }
        }

        public RunStateInformation GetRunStateInformation()
        {
            lock (_lock)
            {
                return new RunStateInformation
                {
                    IsPaused = _paused,
                    SequenceInfo = _current == null ? null : new SequenceInformation { OtherSequenceData = _current.Experiment.Settings }
                };
            }
        }

        public bool IsMsSimulatorConfigured()
        {
            return false;
        }

        // While an AcquireX submission is under way no sequence is started
        public void StartAcquireXExperimentSubmission()
        {
            lock (_lock)
            {
                _submittingAcquireX = true;
            }
        }

        public void EndAcquireXExperimentSubmission()
        {
            lock (_lock)
            {
                _submittingAcquireX = false;
                Monitor.PulseAll(_lock);
            }
        }

        // Group names are shown by an instrument's own display, which the simulated instrument has not
        public void AddGroupInfoMapping(string jobId, (string, IExperiment) groupInfo)
        {
        }

        public void RemoveGroupInfoMapping(List<string> jobIds)
        {
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                Monitor.PulseAll(_lock);
            }
        }

        private void InsertInjections(string jobId, IExperiment experiment, IEnumerable<Guid> injectionIds, out string error)
        {
            lock (_lock)
            {
                if (_current?.JobId != jobId)
                {
                    error = $"Experiment {jobId} is not running";
                    return;
                }

                var ids = injectionIds.ToList();
                var injections = experiment.Injections.Where(i => ids.Contains(i.Id)).ToList();
                injections.ForEach(i => _rawFileNames.Remove(i.Id));
                _current.Pending.RemoveAll(injections.Contains);
                _current.Pending.InsertRange(0, injections);
                Monitor.PulseAll(_lock);
            }

            error = null;
        }

        private void RunSequences()
        {
            while (true)
            {
                Sequence sequence;
                lock (_lock)
                {
                    while (!_disposed && (_paused || _submittingAcquireX || _sequences.Count == 0))
                    {
                        Monitor.Wait(_lock);
                    }

                    if (_disposed)
                    {
                        return;
                    }

                    sequence = _sequences.First.Value;
                    _sequences.RemoveFirst();
                    _current = sequence;

                    // A sequence of injections holds until the run controller has started and resumes it
                    _paused = sequence.Pending.Count != 0;
                }

                Raise(new AcqEventArgs(sequence.JobId, "SequenceStart"));
                RunMethod(sequence, sequence.Experiment.Settings.StartupInstrumentMethod);
                while (TakeNextInjection(sequence, out var injection))
                {
                    RunInjection(sequence.JobId, injection.Id, injection.FullPathToInstrumentMethodFilenameWithExtension);
                }

                RunMethod(sequence, sequence.Experiment.Settings.ShutdownInstrumentMethod);
                lock (_lock)
                {
                    _current = null;
                }

                Raise(new AcqEventArgs(sequence.JobId, "SequenceComplete"));
            }
        }

        // A startup or shutdown method runs like an injection that has no id
        private void RunMethod(Sequence sequence, string method)
        {
            if (!string.IsNullOrWhiteSpace(method))
            {
                WaitWhilePaused();
                RunInjection(sequence.JobId, Guid.Empty, method);
            }
        }

        private bool TakeNextInjection(Sequence sequence, out Injection injection)
        {
            lock (_lock)
            {
                // Paused, it holds even after the last injection: the run controller may insert one again
                WaitWhilePaused();
                injection = _disposed ? null : sequence.Pending.FirstOrDefault();
                if (injection == null)
                {
                    return false;
                }

                sequence.Pending.RemoveAt(0);
                return true;
            }
        }

        private void WaitWhilePaused()
        {
            lock (_lock)
            {
                while (!_disposed && _paused)
                {
                    Monitor.Wait(_lock);
                }
            }
        }

        private void RunInjection(string jobId, Guid injectionId, string method)
        {
            lock (_lock)
            {
                _abort.Reset();
                _currentInjectionId = injectionId;
            }

            try
            {
                if (_abort.Wait(_injectionStepTime))
                {
                    Raise(new AcqInjectionEventArgs(jobId, "SampleAbort", injectionId));
                    return;
                }

                if (!string.IsNullOrWhiteSpace(method) && !File.Exists(method))
                {
                    lock (_lock)
                    {
                        _paused = true;
                    }

                    Raise(new AcqInjectionEventArgs(jobId, "SampleError", injectionId, $"Instrument method {method} not found"));
                    return;
                }

                if (injectionId != Guid.Empty)
                {
                    GetNameOfInjectionRawFile(injectionId); // the raw file it acquires into
                }

                Raise(new AcqInjectionEventArgs(jobId, "SampleAcquire", injectionId));
                Raise(new AcqInjectionEventArgs(jobId, _abort.Wait(_injectionStepTime) ? "SampleAbort" : "SampleComplete", injectionId));
            }
            finally
            {
                lock (_lock)
                {
                    _currentInjectionId = null;
                }
            }
        }

        private void RaiseSamplesDeleted(string jobId, IEnumerable<Injection> injections)
        {
            foreach (var injection in injections)
            {
                Raise(new AcqInjectionEventArgs(jobId, "SampleDeleted", injection.Id));
            }
        }

        private void Raise(AcqEventArgs args)
        {
            _events.OnNext(args);
        }

        private class Sequence
        {
            public Sequence(string jobId, IExperiment experiment)
            {
                JobId = jobId;
                Experiment = experiment;
                Pending = experiment.Injections.ToList();
            }

            public string JobId { get; }

            public IExperiment Experiment { get; }

            public List<Injection> Pending { get; }
        }
    }
}
