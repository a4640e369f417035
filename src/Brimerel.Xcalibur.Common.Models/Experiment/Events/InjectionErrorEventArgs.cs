/*
 * Event data describing an injection error. It names the experiment, the injection and its group,
 * and the WorkflowTiming where the error arose, with a message and a detail message.
 */
using System;
using Brimerel.Xcalibur.Common.Models.Workflow;

namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class InjectionErrorEventArgs : InjectionEventArgsBase
    {
        public InjectionErrorEventArgs(string jobId, string experimentName, string injectionName, string groupId,
            Guid injectionId, int index, WorkflowTiming source, string message, string detailMessage)
            : base(jobId, injectionId, index)
        {
            ExperimentName = experimentName;
            InjectionName = injectionName;
            GroupId = groupId;
            Source = source;
            Message = message;
            DetailMessage = detailMessage;
        }

        public string ExperimentName { get; }

        public string InjectionName { get; }

        public string GroupId { get; }

        public WorkflowTiming Source { get; }

        public string Message { get; }

        public string DetailMessage { get; }

        public override string ToString()
        {
            // For experiment "E", job J1, index 2, injection "S2", group G, source
            // InjectionCompleted and message "timeout" this gives "Injection error in experiment
            // 'E' (job J1), injection 2 'S2' of group G at InjectionCompleted: timeout". A null or
            // empty GroupId drops the " of group" part, and DetailMessage is left out.
            return $"Injection error in experiment '{ExperimentName}' (job {JobId}), injection {Index} '{InjectionName}'" +
                   $"{(string.IsNullOrEmpty(GroupId) ? string.Empty : $" of group {GroupId}")} at {Source}: {Message}";
        }
    }
}
