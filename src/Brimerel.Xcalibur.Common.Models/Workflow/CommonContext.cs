/*
 * Experiment workflow context used by CommonWorkItem, adding nothing to its base.
 */
namespace Brimerel.Xcalibur.Common.Models.Workflow
{
    public class CommonContext : ExperimentWorkflowContextBase
    {
    }
}
