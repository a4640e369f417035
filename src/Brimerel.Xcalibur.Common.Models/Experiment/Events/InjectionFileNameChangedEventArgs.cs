/*
 * Event data carrying the new file name of an injection, with its job, id and index.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class InjectionFileNameChangedEventArgs : InjectionEventArgsBase
    {
        public InjectionFileNameChangedEventArgs(string jobId, Guid injectionId, int index, string fileName)
            : base(jobId, injectionId, index)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
