/*
 * Per-experiment run options: flags, startup and shutdown instrument methods, and a start and end
 * row number.
 */
namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    public class AcquisitionSettings
    {
        public AcquisitionSettings()
        {
        }

        /// <summary>
        /// Copy constructor that assigns each property by hand, so a newly added property also
        /// needs a line here; a null argument throws NullReferenceException.
        /// </summary>
        public AcquisitionSettings(AcquisitionSettings settings)
        {
            IsAcquireXSubmission = settings.IsAcquireXSubmission;
            Priority = settings.Priority;
            ContinueOnError = settings.ContinueOnError;
            StartupInstrumentMethod = settings.StartupInstrumentMethod;
            ShutdownInstrumentMethod = settings.ShutdownInstrumentMethod;
            StartRowNumber = settings.StartRowNumber;
            EndRowNumber = settings.EndRowNumber;
        }

        public bool IsAcquireXSubmission { get; set; }

        public bool Priority { get; set; }

        public bool ContinueOnError { get; set; }

        public string StartupInstrumentMethod { get; set; }

        public string ShutdownInstrumentMethod { get; set; }

        public int StartRowNumber { get; set; }

        public int EndRowNumber { get; set; }
    }
}
