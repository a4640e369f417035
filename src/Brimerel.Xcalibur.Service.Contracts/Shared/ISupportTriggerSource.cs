/*
 * Lets an object be given the trigger source it should use.
 */
namespace Brimerel.Xcalibur.Service.Contracts.Shared
{
    public interface ISupportTriggerSource
    {
        void SetTriggerSource(ITriggerSource triggerSource);
    }
}
