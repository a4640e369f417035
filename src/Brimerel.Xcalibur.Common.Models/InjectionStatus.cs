/*
 * States an injection can be in; new injections start as Pending, and Complete and Completed are
 * separate values.
 */
namespace Brimerel.Xcalibur.Common.Models
{
    public enum InjectionStatus
    {
        Pending,
        Starting,
        Started,
        Running,
        AcquisitionStarted,
        Complete,
        Completed,
        Aborted,
        Error,
        Cutout,
        Stopped,
        Skipping,
        Skipped,
        Canceled,
        Failed,
        Deleted,
        PostProcessingFailed
    }
}
