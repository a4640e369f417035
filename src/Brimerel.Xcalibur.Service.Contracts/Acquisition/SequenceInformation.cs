/*
 * Holds the acquisition settings of the sequence running on the instrument.
 */
using Brimerel.Xcalibur.Common.Models.Experiment;

namespace Brimerel.Xcalibur.Service.Contracts.Acquisition
{
    public class SequenceInformation
    {
        public AcquisitionSettings OtherSequenceData { get; set; }
    }
}
