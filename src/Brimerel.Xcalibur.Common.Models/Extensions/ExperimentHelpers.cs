/*
 * Fills an Experiment or AcqXExperiment from another. Base fields and the AcqX fields are assigned
 * directly, while injections are copied one by one through JSON.
 */
using System.Collections.Generic;
using System.Linq;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Newtonsoft.Json;

namespace Brimerel.Xcalibur.Common.Models.Extensions
{
    public static class ExperimentHelpers
    {
        public static void CopyExperimentBaseData(IExperiment source, Experiment.Experiment target)
        {
            target.JobId = source.JobId;
            target.ExperimentName = source.ExperimentName;
            target.StorageFolder = source.StorageFolder;
            target.ExperimentPath = source.ExperimentPath;
            target.IsChild = source.IsChild;
            // Settings is assigned by reference, so the target and the source share one
            // AcquisitionSettings object.
            target.Settings = source.Settings;
        }

        // Each injection is copied, so a child experiment never changes its parent's injections
        public static void CopyExperimentInjections(IEnumerable<Injection> injections, Experiment.Experiment target)
        {
            // The JSON round trip keeps each Id and copies only what Newtonsoft serializes;
            // RuntimeData values come back as JSON types such as long, double, string or JObject.
            // A null sequence throws ArgumentNullException from Select.
            target.Injections = injections
                .Select(i => JsonConvert.DeserializeObject<Injection>(JsonConvert.SerializeObject(i)))
                .ToList();
        }

        public static void CopyAcqXExperimentData(AcqXExperiment source, AcqXExperiment target)
        {
            // The dictionary is shared with the source, not copied.
            target.GroupParametersDictionary = source.GroupParametersDictionary;
            target.BlankMethod = source.BlankMethod;
            target.Ms2Method = source.Ms2Method;
            target.SelectPycoTemplate = source.SelectPycoTemplate;
        }
    }
}
