/*
 * Contract for the instrument side that the workflow module drives. Through it the module submits
 * experiments, inserts or deletes injections, and pauses, resumes or stops the run. It also
 * answers queries about run state. Instrument events come back through EventStream as
 * AcqEventArgs, while DeleteExperiment lets the instrument call into the service.
 */
using System;
using System.Collections.Generic;
using Brimerel.Xcalibur.Common.Models.Experiment;

namespace Brimerel.Xcalibur.Service.Contracts.Acquisition
{
    public interface IAcquisitionController
    {
        // Raised by the instrument when an experiment is deleted there; answers whether it was deleted
        event Func<string, bool> DeleteExperiment;

        IObservable<AcqEventArgs> EventStream { get; }

        /// <summary>
        /// Reports failure through the bool result, with the reason in errorMessage.
        /// </summary>
        bool Submit(string jobId, IExperiment experiment, out string errorMessage);

        void RemoveSequence(Guid sequenceId);

        bool DeletePendingExperiment(string jobId);

        bool DeleteAllPendingInjections();

        void DeleteInjectionsSkipTo(Guid injectionId);

        /// <summary>
        /// No return value, so a failure is only visible through error.
        /// </summary>
        void InsertInjection(string jobId, IExperiment experiment, Guid injectionId, out string error);

        /// <summary>
        /// Each tuple pairs an injection Guid with a string, and referenceInjectionId names the
        /// existing injection they are placed against.
        /// </summary>
        void InsertInjectionAtReferenceInjection(string jobId, IExperiment experiment,
            List<(Guid, string)> injections, Guid referenceInjectionId, out string error);

        void ExperimentEnded(string jobId);

        string GetNameOfInjectionRawFile(Guid injectionId);

        bool CheckIsInjectionInActiveState();

        bool IsPaused();

        bool Pause();

        void Resume(bool experimentEnded);

        void StopRun();

        RunStateInformation GetRunStateInformation();

        bool IsMsSimulatorConfigured();

        void StartAcquireXExperimentSubmission();

        void EndAcquireXExperimentSubmission();

        /// <summary>
        /// The tuple pairs a string with an experiment and is keyed by job id;
        /// RemoveGroupInfoMapping takes a list of job ids.
        /// </summary>
        void AddGroupInfoMapping(string jobId, (string, IExperiment) groupInfo);

        void RemoveGroupInfoMapping(List<string> jobIds);
    }
}
