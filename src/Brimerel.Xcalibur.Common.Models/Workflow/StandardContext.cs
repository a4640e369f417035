/*
 * Experiment workflow context used by StandardWorkItem, adding nothing to its base.
 */
namespace Brimerel.Xcalibur.Common.Models.Workflow
{
    public class StandardContext : ExperimentWorkflowContextBase
    {
    }
}
