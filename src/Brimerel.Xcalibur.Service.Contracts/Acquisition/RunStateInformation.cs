namespace Brimerel.Xcalibur.Service.Contracts.Acquisition
{
    public class RunStateInformation
    {
        public bool IsPaused { get; set; }

        // The running sequence, null when the instrument is idle
        public SequenceInformation SequenceInfo { get; set; }
    }
}
