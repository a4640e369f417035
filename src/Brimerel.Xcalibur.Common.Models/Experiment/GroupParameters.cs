/*
 * Method names used for one group of an AcqXExperiment.
 */
namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    public class GroupParameters
    {
        public string FullScanMethod { get; set; }

        public string MsnTemplateMethod { get; set; }
    }
}
