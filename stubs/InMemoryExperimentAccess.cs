// Stand-in for the Xcalibur service's experiment store (IExperimentAccess): keeps the experiments in memory.
using System;
using System.Collections.Concurrent;
using System.Linq;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Service.Contracts.DataAccess;

namespace Brimerel.Xcalibur.Stubs
{
    public class InMemoryExperimentAccess : IExperimentAccess
    {
        private readonly ConcurrentDictionary<string, IExperiment> _experiments = new ConcurrentDictionary<string, IExperiment>();

        public void AddExperiment(string jobId, IExperiment experiment)
        {
            _experiments[jobId] = experiment;
        }

        public IExperiment GetExperiment(string jobId)
        {
            return _experiments.TryGetValue(jobId, out var experiment) ? experiment : null;
        }

        public void DeleteExperiment(string jobId)
        {
            _experiments.TryRemove(jobId, out _);
        }

        public void UpdateInjectionStatus(Guid injectionId, InjectionStatus status)
        {
            var injection = FindInjection(injectionId);
            if (injection != null)
            {
                injection.Status = status;
            }
        }

        public void UpdateInjectionFileName(Guid injectionId, string fileName)
        {
            var injection = FindInjection(injectionId);
            if (injection != null)
            {
                injection.RawFileNameWithExtension = fileName;
            }
        }

        private Injection FindInjection(Guid injectionId)
        {
            return _experiments.Values.SelectMany(e => e.Injections).FirstOrDefault(i => i.Id == injectionId);
        }
    }
}
