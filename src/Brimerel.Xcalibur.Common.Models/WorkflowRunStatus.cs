/*
 * States of a workflow run, from Idle through running, pausing and stopping to Disposed.
 */
namespace Brimerel.Xcalibur.Common.Models
{
    public enum WorkflowRunStatus
    {
        Idle,
        Creating,
        Ready,
        Started,
        Running,
        Paused,
        Stopping,
        Stopped,
        Error,
        Disposing,
        Disposed
    }
}
