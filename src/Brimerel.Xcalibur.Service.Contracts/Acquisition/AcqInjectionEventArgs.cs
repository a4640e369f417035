/*
 * Acquisition event for one injection; its constructor gives no way to set OriginalEventArgs, so
 * that stays null, and ErrorMessage is null unless given.
 */
using System;

namespace Brimerel.Xcalibur.Service.Contracts.Acquisition
{
    public class AcqInjectionEventArgs : AcqEventArgs
    {
        public AcqInjectionEventArgs(string jobId, string eventName, Guid injectionId, string errorMessage = null)
            : base(jobId, eventName)
        {
            InjectionId = injectionId;
            ErrorMessage = errorMessage;
        }

        public Guid InjectionId { get; }

        public string ErrorMessage { get; }
    }
}
