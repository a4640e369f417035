/*
 * What a workflow does on error: stop the run or retry the injection.
 */
namespace Brimerel.Xcalibur.Common.Models.Workflow
{
    public enum ErrorActionTypes
    {
        StopRun,
        RetryInjection
    }
}
