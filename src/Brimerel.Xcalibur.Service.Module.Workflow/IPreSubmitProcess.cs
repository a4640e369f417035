/*
 * Declares the steps that derive new experiments from a submitted one: a child experiment for a
 * given group, and startup and shutdown method experiments built from acquisition settings.
 */
namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    using Brimerel.Xcalibur.Common.Models.Experiment;
    public interface IPreSubmitProcess
    {
        IExperiment CreateChildExperiment(IExperiment experiment, string group, bool isMsSimulatorConfigured);
        IExperiment CreateStartupMethodExperiment(AcquisitionSettings settings, IExperiment experiment);
        IExperiment CreateShutdownMethodExperiment(AcquisitionSettings settings, IExperiment experiment);

    }
}
