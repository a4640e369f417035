/*
 * Store of experiments keyed by job id. Injection status and file name updates are addressed by
 * the injection's Guid alone, without a job id.
 */
using System;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;

namespace Brimerel.Xcalibur.Service.Contracts.DataAccess
{
    public interface IExperimentAccess
    {
        void AddExperiment(string jobId, IExperiment experiment);

        IExperiment GetExperiment(string jobId);

        void DeleteExperiment(string jobId);

        void UpdateInjectionStatus(Guid injectionId, InjectionStatus status);

        void UpdateInjectionFileName(Guid injectionId, string fileName);
    }
}
