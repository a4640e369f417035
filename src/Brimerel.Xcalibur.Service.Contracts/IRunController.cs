/*
 * Public contract for submitting and controlling experiments. SubmitExperiment can return several
 * job headers for one experiment, while SubmitOneExperiment returns one and takes an optional
 * group name that defaults to empty. Resume, pause, stop and delete take a job id and answer with
 * a bool. The rest read the current run status, jobs and experiments.
 */
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Service.Contracts
{
    public interface IRunController
    {
        JobItemHeader[] SubmitExperiment(string workflow, IExperiment experiment);

        JobItemHeader SubmitOneExperiment(string workflow, IExperiment experiment, string groupName = "");

        bool ResumeExperiment(string jobId);

        bool PauseExperiment(string jobId);

        bool StopExperiment(string jobId);

        bool DeleteExperiment(string jobId);

        ExperimentRunStatusEventArgs GetCurrentRunStatus();

        IExperiment[] GetCurrentExperiments();

        JobItemHeader[] GetCurrentJobs();

        IExperiment GetExperimentByJobId(string jobId);
    }
}
